/*
 * Drives a kinematic Rigidbody along a chosen slice of a scene spline by turning a time value into
 * a travelled distance, then into a spline parameter, a world position and a heading. Awake
 * measures the slice once, and all motion depends on that result. Each OnTick asks ComputeMotion
 * for distance, speed and direction sign. ComputeMotion hands every mode except Loop to
 * EvaluateLeg, which rebuilds the trapezoid or triangle profile through ComputeLegProfile on each
 * call. OnCollisionStay reads the direction and speed that OnTick stores to push or carry boats,
 * and the selected-object gizmos draw them.
 */
using FishNet.Object;
using UnityEngine;
using UnityEngine.Splines;
using TalbeRen.Boats;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Sahnedeki bir <see cref="SplineContainer"/> üzerinde, seçilen segment (start/end yüzdesi) boyunca
    /// trapez hız profiliyle (ivmelenme → tepe hız → yavaşlama) hareket eden kinematik engel.
    /// Host'ta tick ile sürülür; uç davranışı OneWay/Loop/PingPong/TeleportToStart olabilir.
    /// İsteğe bağlı olarak temas eden botları iter (Push) ya da platform hızına çeker (Drag).
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class SplineObstacle : PhysicsObstacleBase
    {
        /// <summary>
        /// Chooses which branch of ComputeMotion maps local time to a distance; every mode except
        /// Loop reuses the same accelerate–cruise–decelerate leg from EvaluateLeg.
        /// </summary>
        public enum EndBehaviorMode
        {
            /// <summary>Segment sonuna ulaşınca durur. Yön, <see cref="_startPercent"/>/<see cref="_endPercent"/>
            /// sırasından türetilir.</summary>
            OneWay,
            /// <summary>Kesintisiz döngü — mesafe segment uzunluğuna göre sarılır; yavaşlama kullanılmaz.</summary>
            Loop,
            /// <summary>Uçtan uca gidip gelir.</summary>
            PingPong,
            /// <summary>Uçta durur ve başa ışınlanıp aynı yönde yeniden başlar.</summary>
            TeleportToStart
        }

        /// <summary>
        /// Read only in OnCollisionStay, and only while _affectBoats is on.
        /// </summary>
        public enum BoatEffectMode
        {
            /// <summary>Temas eden bota hareket yönünde itki uygular.</summary>
            Push,
            /// <summary>Temas eden botun hızını platformun o anki hızına doğru çeker.</summary>
            Drag
        }
        // ---- Spline Kaynağı ----
        [Header("Spline (Sahne Nesnesi)")]
        [Tooltip("Yolu tanımlayan SplineContainer — tasarımcının SAHNEDE çizdiği spline. Prefab bunu içinde " +
                 "SAKLAYAMAZ (bir prefab sahne nesnesine referans veremez); her yerleştirmede Inspector'dan " +
                 "elle atanmalıdır. Atanmamışsa engel bir kez uyarı loglar ve idle kalır.")]
        [SerializeField] private SplineContainer _spline;

        /// <summary>
        /// Both percents are measured once by ValidateAndCacheSpline; later edits still move the
        /// lerp endpoints in OnTick but do not update the cached segment length.
        /// </summary>
        [Header("Aktif Segment (spline yüzdesi, 0..1)")]
        [Tooltip("Hareketin BAŞLADIĞI spline parametresi. Örn. 0.2 = spline'ın %20'si.")]
        [SerializeField, Range(0f, 1f)] private float _startPercent = 0f;
        /// <summary>
        /// Reversal works because OnTick lerps from start to end by the normalized distance, and
        /// the same order gives the sign that flips the tangent.
        /// </summary>
        [Tooltip("Hareketin BİTTİĞİ spline parametresi. startPercent'ten KÜÇÜK de olabilir — bu durumda " +
                 "engel spline üzerinde TERS yönde hareket eder (ekstra kod gerekmez, yön işareti otomatik " +
                 "türer).")]
        [SerializeField, Range(0f, 1f)] private float _endPercent = 1f;

        /// <summary>
        /// Added to the time passed to OnTick before any motion is computed; in PingPong, offsets
        /// that differ by one leg duration put two instances at mirrored distances of the same
        /// cycle.
        /// </summary>
        [Header("Çoklu Örnek (aynı spline üzerinde)")]
        [Tooltip("Zaman ekseninde faz kaydırma (sn) — aynı spline üzerinde birden çok örneği birbirinden " +
                 "ARALIKLI tutmak için (Piston/RotorArm'daki _phase alanıyla AYNI desen). Her örnek " +
                 "FARKLI bir değer alırsa aynı spline'da eşit aralıklı birden fazla engel çalıştırılabilir.")]
        [SerializeField] private float _phaseOffset = 0f;

        /// <summary>
        /// Cruise speed of the full trapezoid; on short segments the profile never reaches it and
        /// ComputeLegProfile lowers the peak.
        /// </summary>
        [Header("Hareket Profili")]
        [Tooltip("Tepe hız (birim/sn).")]
        [SerializeField, Min(0.01f)] private float _speed = 4f;
        /// <summary>
        /// All three profile values are clamped again to at least 0.01 where they are used, so a
        /// zero set from script cannot divide by zero.
        /// </summary>
        [Tooltip("İvme (birim/sn²) — durgun konumdan tepe hıza çıkış süresini belirler.")]
        [SerializeField, Min(0.01f)] private float _acceleration = 6f;
        [Tooltip("Yavaşlama (birim/sn²) — tepe hızdan uç noktada durmaya kadar geçen süreyi belirler. " +
                 "(Loop modu bunu KASITLI olarak YOK SAYAR — bkz. Uç Davranışı.)")]
        [SerializeField, Min(0.01f)] private float _deceleration = 6f;

        [Header("Yön Hizalama")]
        [Tooltip("Açık: gövde spline teğetine (o anki hareket yönüne) döner.")]
        [SerializeField] private bool _rotateToPath = true;
        /// <summary>
        /// Used as turnSmoothness × tick delta, clamped to 0..1, as the per-tick slerp fraction; 8
        /// with a 0.02 s delta turns 16% of the remaining angle each tick, and any value of at
        /// least 1/delta snaps at once.
        /// </summary>
        [Tooltip("Dönüş yumuşaklığı — saniyede yakınsama oranı. Yüksek = hedef yöne hızla kilitlenir " +
                 "(az yumuşama). Düşük = yavaşça döner. 0 = asla dönmez (Awake anındaki yönde donar kalır).")]
        [SerializeField, Min(0f)] private float _turnSmoothness = 8f;

        // ---- Uç Davranışı ----
        [Header("Uç Davranışı")]
        [Tooltip("OneWay: durur. Loop: kesintisiz sarar. PingPong: gidip gelir. " +
                 "TeleportToStart: durup başa ışınlanır.")]
        [SerializeField] private EndBehaviorMode _endBehavior = EndBehaviorMode.PingPong;

        // ---- Bot Etkileşimi ----
        [Header("Bot Etkileşimi (Host-only)")]
        [Tooltip("Açık: temas eden bota HOST-ONLY ek kuvvet uygulanır (Push/Drag). Kapalı (varsayılan): " +
                 "engel yalnız kinematik PhysX çarpışmasıyla botu iter, ekstra kuvvet uygulanmaz.")]
        [SerializeField] private bool _affectBoats = false;
        /// <summary>
        /// Push applies _boatForce × delta as an impulse on each contact callback, so it acts like
        /// a steady force of _boatForce; Drag uses the same product as a lerp fraction toward the
        /// platform velocity.
        /// </summary>
        [Tooltip("Push modunda itki büyüklüğü; Drag modunda botun hızını platform hızına çekme oranı (1/sn).")]
        [SerializeField, Min(0f)] private float _boatForce = 10f;
        [Tooltip("Push: hareket yönünde itki. Drag: botu platform hızına doğru çekip 'taşır'.")]
        [SerializeField] private BoatEffectMode _boatEffectMode = BoatEffectMode.Push;

        /// <summary>
        /// Cached in Awake; when it is null OnTick does nothing.
        /// </summary>
        private Rigidbody _rb;
        /// <summary>
        /// Set only by ValidateAndCacheSpline; false makes OnTick return before moving.
        /// </summary>
        private bool _hasValidSpline;
        /// <summary>
        /// Never reset, so at most one validation warning is logged per instance.
        /// </summary>
        private bool _warnedInvalidSpline;
        /// <summary>
        /// Approximate arc length of the active segment in world units; OnTick divides by it to
        /// turn a distance into a 0..1 position.
        /// </summary>
        private float _segmentLength;
        /// <summary>
        /// Smoothed rotation carried between ticks; each slerp starts from this value rather than
        /// from the transform, and it is applied even on ticks where no new target is found.
        /// </summary>
        private Quaternion _currentRot;

        // Teğet sıfıra yakın olduğunda kullanılan son geçerli hareket yönü.
        private Vector3 _lastValidDir;

        // Son tick'teki hareket yönü/hızı — bot etkileşimi ve gizmo çizimi bunları okur.
        private Vector3 _currentMoveDirection;
        /// <summary>
        /// Always non-negative, because Loop and the leg profile return speed magnitudes and
        /// direction is carried separately.
        /// </summary>
        private float _currentSpeed;

        /// <summary>Platformun son tick'teki hareket yönü (normalize).</summary>
        public Vector3 CurrentMoveDirection => _currentMoveDirection;
        /// <summary>
        /// Speed along the path from the last OnTick, in units per second.
        /// </summary>
        public float CurrentSpeed => _currentSpeed;

        /// <summary>
        /// Configures the body, seeds the heading state from the placed transform and measures the
        /// spline once.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _rb = GetComponent<Rigidbody>();
            if (_rb != null)
            {
                // Kinematic so that MovePosition and MoveRotation set its pose exactly and
                // contacts push other bodies without pushing this one back.
                _rb.isKinematic = true;
                _rb.useGravity = false;
                // Interpolation smooths rendering between steps because the pose is only set on
                // ticks; speculative continuous detection lets a fast kinematic body register
                // contacts between steps.
                _rb.interpolation = RigidbodyInterpolation.Interpolate;
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            }

            // Seeding both directions from the transform means that a degenerate tangent, or a
            // smoothness of zero, keeps the placed heading.
            _currentRot = transform.rotation;
            _lastValidDir = transform.forward;
            _currentMoveDirection = transform.forward;

            // This is the only call site, so the validity flag and segment length are fixed for
            // the instance's lifetime.
            ValidateAndCacheSpline();
        }

        /// <summary>
        /// Each early return leaves _hasValidSpline false, so any failed check idles the obstacle
        /// permanently.
        /// </summary>
        private void ValidateAndCacheSpline()
        {
            _hasValidSpline = false;
            if (_spline == null)
            {
                WarnInvalidOnce($"[SplineObstacle] '{name}': _spline atanmamış — engel idle kalacak.");
                return;
            }

            Spline spline = _spline.Spline;
            // At least two knots are needed for a curve with any length.
            if (spline == null || spline.Count < 2)
            {
                WarnInvalidOnce($"[SplineObstacle] '{name}': spline en az 2 knot içermeli — engel idle kalacak.");
                return;
            }

            // Equal percents would give a zero-length segment and a division by zero in OnTick.
            if (Mathf.Approximately(_startPercent, _endPercent))
            {
                WarnInvalidOnce($"[SplineObstacle] '{name}': startPercent == endPercent — hareket " +
                                "mesafesi sıfır, engel idle kalacak.");
                return;
            }

            // The order of the percents does not change the result, since chord lengths are summed
            // as distances.
            _segmentLength = EstimateArcLength(_startPercent, _endPercent);
            if (_segmentLength <= 0.0001f)
            {
                WarnInvalidOnce($"[SplineObstacle] '{name}': aktif segmentin yay-uzunluğu ~0 — engel idle kalacak.");
                return;
            }

            _hasValidSpline = true;
        }

        /// <summary>
        /// One-shot logger shared by all checks; only the first failing message is ever shown.
        /// </summary>
        private void WarnInvalidOnce(string message)
        {
            if (_warnedInvalidSpline) return;
            _warnedInvalidSpline = true;
            Debug.LogWarning(message, this);
        }

        /// <summary>Aktif segmentin yay-uzunluğu — spline parametresi <c>t</c> uzunlukla doğrusal
        /// eşleşmediği için segment boyunca 48 eşit parametre örneğiyle parçalı-doğrusal olarak ölçülür.</summary>
        private float EstimateArcLength(float fromT, float toT)
        {
            // Endpoints are clamped even though the fields are ranged 0..1, so values set from
            // script outside that range only measure the in-range part.
            Vector3 prev = _spline.EvaluatePosition(Mathf.Clamp01(fromT));
            float total = 0f;
            const int SAMPLES = 48;
            for (int i = 1; i <= SAMPLES; i++)
            {
                // Steps are uniform in t, not in distance; with 48 samples on a 0.2–0.8 segment
                // each step is 0.0125 of t. Chords slightly underestimate curved length, so
                // normalized positions are approximate.
                float t = fromT + ((toT - fromT) * (i / (float)SAMPLES));
                Vector3 cur = _spline.EvaluatePosition(Mathf.Clamp01(t));
                total += Vector3.Distance(prev, cur);
                prev = cur;
            }
            return total;
        }

        /// <summary>
        /// Order per call: time plus phase, then profile distance, normalized 0..1 position, spline
        /// parameter and position, then heading from the tangent at that same parameter, then
        /// optional rotation.
        /// </summary>
        protected override void OnTick(int tick, float dt, float time)
        {
            // Idle instances never update direction or speed, so boats touching them see the Awake
            // heading and zero speed.
            if (!_hasValidSpline || _rb == null) return;

            float localTime = time + _phaseOffset;

            ComputeMotion(localTime, out float distance, out float speed, out float directionSign);

            // The clamp keeps rounding at the ends in range; distance 8 on a 10-unit segment gives
            // 0.8, which with start 0.2 and end 0.6 lerps to t = 0.52.
            float normalizedPos = Mathf.Clamp01(distance / _segmentLength);

            // Segment içindeki konumu spline parametresine çevir.
            float splineT = Mathf.Clamp01(Mathf.Lerp(_startPercent, _endPercent, normalizedPos));

            Vector3 targetWorldPos = _spline.EvaluatePosition(splineT);
            // MovePosition rather than a transform write lets the physics step treat the change as
            // motion for contacts and interpolation.
            _rb.MovePosition(targetWorldPos);

            // Hareket yönü: teğet, yön işaretiyle çarpılır; teğet sıfıra yakınsa son geçerli yön kullanılır.
            Vector3 tangent = _spline.EvaluateTangent(splineT);
            // The tangent points toward increasing spline t, so the sign reverses it when
            // endPercent is below startPercent or on a PingPong return leg.
            Vector3 travelDir = tangent.sqrMagnitude > 0.0001f
                ? tangent.normalized * directionSign
                : _lastValidDir;
            // Only non-degenerate directions are stored, so the fallback is never zero.
            if (travelDir.sqrMagnitude > 0.0001f)
            {
                _lastValidDir = travelDir;
            }

            _currentMoveDirection = travelDir;
            _currentSpeed = speed;

            if (_rotateToPath)
            {
                if (travelDir.sqrMagnitude > 0.0001f)
                {
                    // Yön dikeye paralelse LookRotation için alternatif up vektörü kullan.
                    Vector3 safeUp = Mathf.Abs(Vector3.Dot(travelDir.normalized, Vector3.up)) > 0.999f
                        ? Vector3.forward
                        : Vector3.up;
                    Quaternion targetRot = Quaternion.LookRotation(travelDir, safeUp);

                    // The clamp keeps large deltas from overshooting the target rotation.
                    float clampedSlerpFactor = Mathf.Clamp01(_turnSmoothness * dt);
                    _currentRot = Quaternion.Slerp(_currentRot, targetRot, clampedSlerpFactor);
                }
                // Applied even when no new target was computed, so the body holds its smoothed
                // rotation.
                _rb.MoveRotation(_currentRot);
            }
        }

        /// <summary>Uç davranışına göre verilen yerel zamandaki segment mesafesi, hız ve yön işareti.</summary>
        private void ComputeMotion(float localTime, out float distance, out float speed, out float directionSign)
        {
            // Yön işareti endPercent – startPercent sırasından türetilir.
            float sign = Mathf.Sign(_endPercent - _startPercent);

            // Every branch assigns all three outputs; distance is always measured from the segment
            // start in travel order.
            switch (_endBehavior)
            {
                case EndBehaviorMode.OneWay:
                    distance = EvaluateLeg(localTime, out speed);
                    directionSign = sign;
                    break;

                case EndBehaviorMode.TeleportToStart:
                {
                    float legDuration = ComputeLegDuration();
                    // Repeat restarts the leg every legDuration, so the body jumps back to the
                    // start after reaching the end. With speed 4, acceleration and deceleration 6
                    // and a 10-unit segment, the leg lasts about 3.167 s, and local time 7 becomes
                    // 0.667 into a new leg.
                    float wrappedTime = legDuration > 0f ? Mathf.Repeat(localTime, legDuration) : 0f;
                    distance = EvaluateLeg(wrappedTime, out speed);
                    directionSign = sign;
                    break;
                }

                case EndBehaviorMode.PingPong:
                {
                    float legDuration = ComputeLegDuration();
                    // A full cycle is out and back with the same leg profile each way.
                    float period = legDuration * 2f;
                    float cycleTime = period > 0f ? Mathf.Repeat(localTime, period) : 0f;
                    // Exactly legDuration counts as outward, where EvaluateLeg already returns the
                    // full length, so the switch between legs is continuous.
                    if (cycleTime <= legDuration)
                    {
                        // Gidiş.
                        distance = EvaluateLeg(cycleTime, out speed);
                        directionSign = sign;
                    }
                    else
                    {
                        // Dönüş — aynı profil, ters yön; mesafe segment sonundan geriye sayılır.
                        float returnTime = cycleTime - legDuration;
                        float returnSpeed;
                        float returnProgress = EvaluateLeg(returnTime, out returnSpeed);
                        // With the 10-unit leg, local time 4 gives returnTime 0.833, progress 2.0
                        // and distance 8.
                        distance = _segmentLength - returnProgress;
                        directionSign = -sign;
                        speed = returnSpeed;
                    }
                    break;
                }

                // Acceleration happens once from local time 0, after which speed stays at cruise.
                // Distance wraps, so the body jumps from the segment end to its start unless those
                // points coincide. At local time 10, ta is 0.667 and sa is 1.333, so distance
                // 38.667 wraps to 8.667.
                default: // Loop
                {
                    // İvmelenip tepe hızda sürekli ilerler; mesafe segment uzunluğuna göre sarılır.
                    float accel = Mathf.Max(0.01f, _acceleration);
                    float cruise = Mathf.Max(0.01f, _speed);
                    float ta = cruise / accel;
                    float sa = 0.5f * accel * ta * ta;

                    if (localTime < ta)
                    {
                        distance = 0.5f * accel * localTime * localTime;
                        speed = accel * Mathf.Max(0f, localTime);
                    }
                    else
                    {
                        distance = sa + cruise * (localTime - ta);
                        speed = cruise;
                    }

                    distance = Mathf.Repeat(distance, _segmentLength);
                    directionSign = sign;
                    break;
                }
            }
        }

        /// <summary>Tek yön geçidinin toplam süresi.</summary>
        private float ComputeLegDuration()
        {
            // Only the duration is used; the other outputs are discarded.
            ComputeLegProfile(
                out float ta, out float sa,
                out float tc, out float sc,
                out float td, out float sd,
                out float legDuration, out float peakSpeed);
            return legDuration;
        }

        /// <summary>Tek yön geçidinin (0 → <c>_segmentLength</c>) hız profili: ivmelenme, sabit hız ve
        /// yavaşlama evrelerinin süre/mesafeleri. Segment ivmelenme + yavaşlama mesafesinden kısaysa profil
        /// üçgendir ve tepe hız buna göre düşürülür.</summary>
        private void ComputeLegProfile(
            out float ta, out float sa,
            out float tc, out float sc,
            out float td, out float sd,
            out float legDuration, out float peakSpeed)
        {
            // These clamps repeat the Min attributes so that values set from script still avoid
            // division by zero.
            float accel = Mathf.Max(0.01f, _acceleration);
            float decel = Mathf.Max(0.01f, _deceleration);
            float cruise = Mathf.Max(0.01f, _speed);
            float len = Mathf.Max(0f, _segmentLength);
            float accelTime = cruise / accel;
            float accelDist = 0.5f * accel * accelTime * accelTime;
            float decelTime = cruise / decel;
            float decelDist = 0.5f * decel * decelTime * decelTime;

            // With speed 4 and acceleration and deceleration 6, each ramp needs 1.333 units, or
            // 2.667 in total, so a 10-unit segment gets a trapezoid and a 2-unit one gets a
            // triangle.
            if (accelDist + decelDist >= len)
            {
                // Üçgen profil: tepe hıza ulaşılmaz, ivmelenme + yavaşlama mesafesi segment uzunluğuna eşit.
                peakSpeed = Mathf.Sqrt(2f * len * accel * decel / (accel + decel));
                // The peak solves a·ta²/2 + d·td²/2 = len with ta = v/a and td = v/d; for 2 units
                // v = sqrt(12) ≈ 3.46, ta = td ≈ 0.577 and the leg takes about 1.155 s.
                ta = peakSpeed / accel;
                sa = 0.5f * accel * ta * ta;
                td = peakSpeed / decel;
                // Taking the remainder keeps sa + sd exactly equal to len despite rounding.
                sd = len - sa;
                sc = 0f;
                tc = 0f;
            }
            else
            {
                // Tam trapez: tepe hız = cruise, aradaki mesafe sabit hızla geçilir.
                peakSpeed = cruise;
                ta = accelTime;
                sa = accelDist;
                td = decelTime;
                sd = decelDist;
                // For 10 units, sc = 7.333, tc = 1.833 and legDuration ≈ 3.167 s.
                sc = len - accelDist - decelDist;
                tc = sc / cruise;
            }
            // Zero length falls into the triangle branch with peak 0 and zero duration, which
            // EvaluateLeg treats as no motion.
            legDuration = ta + tc + td;
        }

        /// <summary>Verilen yerel zamanda tek yön geçidinde kat edilen mesafe ve o anki hız.</summary>
        private float EvaluateLeg(float t, out float speedOut)
        {
            ComputeLegProfile(
                out float ta, out float sa,
                out float tc, out float sc,
                out float td, out float sd,
                out float legDuration, out float peakSpeed);

            if (legDuration <= 0f || _segmentLength <= 0f)
            {
                speedOut = 0f;
                return 0f;
            }

            // Non-positive time, which a negative phase offset can give in OneWay, holds the body
            // at the segment start.
            if (t <= 0f)
            {
                speedOut = 0f;
                return 0f;
            }
            // Past the leg, OneWay holds the body at the end with zero speed.
            if (t >= legDuration)
            {
                speedOut = 0f;
                return _segmentLength;
            }

            float accel = Mathf.Max(0.01f, _acceleration);
            float decel = Mathf.Max(0.01f, _deceleration);

            // Phase tests use the profile's own times, so a triangle (tc = 0) goes straight from
            // accelerating to decelerating.
            if (t < ta)
            {
                // İvmelenme evresi.
                speedOut = accel * t;
                return 0.5f * accel * t * t;
            }
            if (t < ta + tc)
            {
                // Tepe hız evresi.
                speedOut = peakSpeed;
                return sa + peakSpeed * (t - ta);
            }

            // Yavaşlama evresi.
            float dt = t - ta - tc;
            // Max keeps rounding at the very end from giving a slightly negative speed.
            speedOut = Mathf.Max(0f, peakSpeed - decel * dt);
            // At t = 3.0 on the 10-unit leg, dt is 0.5, speed is 1.0 and distance is 1.333 + 7.333
            // + 2.0 − 0.75 = 9.917.
            return sa + sc + peakSpeed * dt - 0.5f * decel * dt * dt;
        }

        /// <summary>Botla temasta ek etki (opsiyonel, host-only) — <see cref="_boatEffectMode"/>:
        /// Push = itki; Drag = botun hızını platform hızına çekerek platformun "üstünde taşınma" hissi.</summary>
        private void OnCollisionStay(Collision collision)
        {
            // Effects apply only when the boat reports IsServerInitialized; otherwise the contact
            // is left to the physics solver.
            if (!_affectBoats || collision == null) return;

            // GetComponentInParent resolves a hit on any child collider to the boat component
            // above it.
            NetworkBoat boat = collision.collider.GetComponentInParent<NetworkBoat>();
            if (boat == null || !boat.IsServerInitialized) return;

            Rigidbody boatRb = boat.Rigidbody;
            if (boatRb == null) return;

            // The tick delta keeps the per-callback amount matched to the networked tick when the
            // boat is spawned, with the fixed step as fallback.
            float dt = boat.IsSpawned ? (float)boat.TimeManager.TickDelta : Time.fixedDeltaTime;

            switch (_boatEffectMode)
            {
                case BoatEffectMode.Push:
                    // Force 10 with a 0.02 s delta gives an impulse of 0.2 per callback along the
                    // last move direction.
                    boatRb.AddForce(_currentMoveDirection * (_boatForce * dt), ForceMode.Impulse);
                    break;

                case BoatEffectMode.Drag:
                {
                    // Botun hızını platformun o anki spline hızına doğru yakınsat.
                    Vector3 platformVel = _currentMoveDirection * _currentSpeed;
                    // Force 10 with a 0.02 s delta closes 20% of the gap to the platform velocity
                    // per callback; an idle platform has speed 0 and so pulls the boat toward
                    // rest.
                    boatRb.linearVelocity = Vector3.Lerp(boatRb.linearVelocity, platformVel, Mathf.Clamp01(_boatForce * dt));
                    break;
                }
            }
        }

        // ---- Gizmos ----

        private void OnDrawGizmosSelected()
        {
            // Unlike OnTick, the gizmos ignore the validation flag and draw even with a single
            // knot.
            if (_spline == null) return;
            Spline spline = _spline.Spline;
            if (spline == null || spline.Count < 1) return;

            // Spline'ın başı/sonu.
            Vector3 startPos = _spline.EvaluatePosition(0f);
            Vector3 endPos = _spline.EvaluatePosition(1f);
            GizmoSphere(startPos, 0.35f, new Color(0.2f, 1f, 0.4f, 0.9f));
            GizmoSphere(endPos, 0.35f, new Color(1f, 0.3f, 0.3f, 0.9f));

            // The active segment is drawn as 24 chords in t from start to end, so a reversed
            // segment is traced backwards.
            Vector3 prev = _spline.EvaluatePosition(Mathf.Clamp01(_startPercent));
            Color prevColor = Gizmos.color;
            // Aktif segment.
            Gizmos.color = new Color(1f, 0.85f, 0.1f, 0.9f);
            const int GIZMO_SAMPLES = 24;
            for (int i = 1; i <= GIZMO_SAMPLES; i++)
            {
                float t = _startPercent + ((_endPercent - _startPercent) * (i / (float)GIZMO_SAMPLES));
                Vector3 cur = _spline.EvaluatePosition(Mathf.Clamp01(t));
                Gizmos.DrawLine(prev, cur);
                prev = cur;
            }
            Gizmos.color = prevColor;

            // Hareket yönü oku — oyunda anlık yön, editörde segment başındaki teğet.
            Vector3 arrowOrigin = Application.isPlaying ? transform.position : _spline.EvaluatePosition(Mathf.Clamp01(_startPercent));
            Vector3 arrowDir;
            if (Application.isPlaying && _currentMoveDirection.sqrMagnitude > 0.0001f)
            {
                arrowDir = _currentMoveDirection;
            }
            else
            {
                Vector3 tangent = _spline.EvaluateTangent(Mathf.Clamp01(_startPercent));
                arrowDir = tangent.sqrMagnitude > 0.0001f ? tangent.normalized * Mathf.Sign(_endPercent - _startPercent) : Vector3.zero;
            }

            if (arrowDir.sqrMagnitude > 0.0001f)
            {
                GizmoArrow(arrowOrigin, arrowDir.normalized * 2f, new Color(0.2f, 0.6f, 1f, 0.95f));
            }

            if (_affectBoats && arrowDir.sqrMagnitude > 0.0001f)
            {
                // Arrow length is 1 plus 5% of _boatForce, capped at 3 extra, so a force of 10
                // draws 1.5 units.
                float forceVisual = 1f + Mathf.Clamp(_boatForce * 0.05f, 0f, 3f);
                GizmoArrow(arrowOrigin + (Vector3.up * 0.5f), arrowDir.normalized * forceVisual, new Color(1f, 0.5f, 0f, 0.95f));
            }
        }
    }
}
