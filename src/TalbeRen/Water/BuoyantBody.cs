/*
 * Floats a rigidbody by Archimedes' principle. The body's volume is its mass divided by
 * _bodyDensity, split evenly over local sample points, and each point below the water surface
 * pushes along a smoothed surface normal in proportion to its depth. The water comes from channels
 * entered through EnterChannel/ExitChannel, which are reference-counted so overlapping triggers
 * stack. Without such a channel, it comes from a WaterSystem query made at most once per rendered
 * frame. FixedUpdate calls ApplyBuoyancy each step unless DrivenExternally is set, and beyond lift
 * it adds point drag, angular damping, a dive brake, an upright spring torque with free yaw and an
 * angular speed cap.
 */
using UnityEngine;
using TalbeRen.Boats;

namespace TalbeRen.Water
{
    /// <summary>
    /// GERÇEK KALDIRMA KUVVETİ (Arşimet) — gövdeye eklenir, tüm bot tiplerinde AYNI fizik.
    /// Kaldırmayı içinde bulunduğu su kanalından (trigger ile girilen ya da su sisteminden sorgulanan)
    /// alınan yüzey yüksekliğinden üretir.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuoyantBody : MonoBehaviour
    {
        /// <summary>
        /// When left empty, Awake fills this from the same GameObject; with no rigidbody, Current
        /// returns null and ApplyBuoyancy does nothing.
        /// </summary>
        [SerializeField] Rigidbody _rb;

        [Header("Yoğunluk (Arşimet)")]
        [Tooltip("Obje yoğunluğu (kg/m³). WaterChannel su yoğunluğundan KÜÇÜKSE yüzer, BÜYÜKSE batar. "
               + "Hacim = rigidbody kütlesi / bu yoğunluk → OYUN KÜTLESİ korunur. Botlar ~450, su 1000.")]
        [SerializeField, Min(1f)] float _bodyDensity = 450f;
        [Tooltip("Kuvvete tam katkı için gereken batık derinlik (m). Üstünde doygunluk.")]
        [SerializeField, Min(0.05f)] float _maxDepth = 1f;

        [Header("Su sürtünmesi")]
        [SerializeField, Min(0f)] float _linearDrag = 1.2f;
        [SerializeField, Range(0f, 1f)] float _angularDrag = 0.35f;
        [Tooltip("Hızlı suya girişte DALIŞ freni: batıkken AŞAĞI hızı, en derin batış oranıyla ölçekli güçle "
               + "söndürür → yüksek hızda derine dalıp batmayı önler. 0 = kapalı. Normal yüzmede dikey hız "
               + "küçük olduğundan etkisi ihmal edilir.")]
        [SerializeField, Min(0f)] float _diveBrake = 8f;

        [Header("Denge — dik durma (hızda ters dönmeyi engeller)")]
        [Tooltip("Dik-tutma yay torku: bot yan/ters yatınca dünya-yukarısına döndürür. 0 = kapalı. YAW (dönüş) serbest kalır.")]
        [SerializeField, Min(0f)] float _uprightTorque = 20f;
        [Tooltip("Dik-tutma sönümü: pitch/roll salınımını keser (çok düşük = zıplar).")]
        [SerializeField, Min(0f)] float _uprightDamping = 3f;
        [Tooltip("Kütle merkezi Y (yerel). Buoyancy noktalarının ALTINA → bot BOTTOM-HEAVY, kendiliğinden dik durur "
               + "(hızda/çarpmada devrilmez). Botlar için ~-0.7. Gemi omurgası (keel) etkisi.")]
        [SerializeField] float _centerOfMassY = -0.7f;

        [Header("Yumuşatma / limitler (kafayı yeme + beklenmedik hareket önleme)")]
        [Tooltip("Su yüzeyi normalinin dikeyden MAX eğimi (derece). Dik/gürültülü yerlerde aşırı yanal kuvveti keser.")]
        [SerializeField, Range(0f, 60f)] float _maxSurfaceTilt = 20f;
        [Tooltip("Normal yumuşatma (0-1). Düşük = daha yumuşak/az jitter.")]
        [SerializeField, Range(0.02f, 1f)] float _normalSmooth = 0.1f;
        [Tooltip("Maks açısal hız (rad/s). Bot fırıl fırıl dönüp kafayı yemesin. 0 = limit yok.")]
        [SerializeField, Min(0f)] float _maxAngularSpeed = 2.5f;

        [Header("Örnek noktalar (yerel, hull hacmini temsil eder)")]
        [SerializeField] Vector3[] _points = new Vector3[]
        {
            new Vector3(-0.75f, -0.15f, -0.75f), new Vector3( 0.75f, -0.15f, -0.75f),
            new Vector3(-0.75f, -0.15f,  0.75f), new Vector3( 0.75f, -0.15f,  0.75f),
            new Vector3( 0,     -0.15f,  0)
        };

        // Girilen kanallar: kaç trigger ile içinde olunduğu ve giriş sırası.
        readonly System.Collections.Generic.Dictionary<WaterChannel, int> _channelRefs =
            new System.Collections.Generic.Dictionary<WaterChannel, int>();
        /// <summary>
        /// Keeps channels in first-entry order so that, when the active channel is left, the most
        /// recently entered one still occupied takes over.
        /// </summary>
        readonly System.Collections.Generic.List<WaterChannel> _channelOrder = new System.Collections.Generic.List<WaterChannel>();

        /// <summary>
        /// The active entered channel, which takes priority over any WaterSystem sample.
        /// </summary>
        WaterChannel _channel;
        bool _comInit;
        bool _boatBody;
        /// <summary>
        /// Frame stamp for the _sampled cache; -1 forces a query on the first access.
        /// </summary>
        int _sampledFrame = -1;

        Vector3 _smoothNormal = Vector3.up;
        /// <summary>true iken FixedUpdate kaldırmayı uygulamaz; dışarıdaki sürücü ApplyBuoyancy'yi kendisi çağırır.</summary>
        public bool DrivenExternally { get; set; }

        /// <summary>Hacim hesabında rigidbody kütlesi yerine kullanılacak kütle. 0 = rigidbody kütlesi.</summary>
        public float DisplacementMass { get; set; }

        /// <summary>Girilen kanal; yoksa su sisteminden kare başına bir kez sorgulanan su.</summary>
        WaterChannel Current
        {
            // Several FixedUpdate steps can run within one rendered frame, and all of them reuse
            // the same sample, which was taken at the position of the first access.
            get
            {
                if (_channel != null) return _channel;
                if (_rb == null) return null;
                // Kare başına EN FAZLA BİR kez sorgula.
                if (_sampledFrame != Time.frameCount)
                {
                    _sampledFrame = Time.frameCount;
                    WaterSystem.TrySampleWater(transform.position, out _, out _sampled);
                }
                return _sampled;
            }
        }
        public bool InWater => Current != null;
        public WaterChannel Channel => Current;
        /// <summary>
        /// Setters clamp the same way as the Min attributes, so code cannot push density below 1 or
        /// drag below 0.
        /// </summary>
        public float BodyDensity { get => _bodyDensity; set => _bodyDensity = Mathf.Max(1f, value); }
        public float LinearDrag { get => _linearDrag; set => _linearDrag = Mathf.Max(0f, value); }

        const float DebugArrowScale = 0.15f;

        /// <summary>
        /// Last WaterSystem result, valid only while _sampledFrame equals Time.frameCount.
        /// </summary>
        WaterChannel _sampled = null;

        void Awake()
        {
            // Marks hull bodies, which get the 0.12 m extra depth and the centre-height fallback
            // in ApplyBuoyancy.
            _boatBody = GetComponent<NetworkBoat>() != null;
            if (_rb == null) _rb = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Entering a channel always makes it active, even when it is already counted, so the
        /// newest trigger wins.
        /// </summary>
        public void EnterChannel(WaterChannel channel)
        {
            if (channel == null) return;
            if (_channelRefs.TryGetValue(channel, out int refs))
                _channelRefs[channel] = refs + 1;
            else
            {
                _channelRefs.Add(channel, 1);
                _channelOrder.Add(channel);
            }
            _channel = channel;
        }

        /// <summary>
        /// An exit for a channel that was never counted, for example one arriving after OnDisable
        /// cleared the tables, is ignored.
        /// </summary>
        public void ExitChannel(WaterChannel channel)
        {
            if (channel == null || !_channelRefs.TryGetValue(channel, out int refs)) return;

            if (refs > 1)
            {
                _channelRefs[channel] = refs - 1;
                return;
            }

            _channelRefs.Remove(channel);
            _channelOrder.Remove(channel);
            if (_channel == channel)
                _channel = LastActiveChannel();
        }

        /// <summary>
        /// Walks from the newest entry backwards and prunes entries that are null (destroyed) or no
        /// longer counted; returns null when none remain, which hands control back to WaterSystem
        /// sampling.
        /// </summary>
        WaterChannel LastActiveChannel()
        {
            for (int i = _channelOrder.Count - 1; i >= 0; i--)
            {
                WaterChannel channel = _channelOrder[i];
                if (channel != null && _channelRefs.ContainsKey(channel))
                    return channel;
                _channelOrder.RemoveAt(i);
            }
            return null;
        }

        /// <summary>
        /// Forgets all channels, so after re-enabling, the body relies on WaterSystem sampling
        /// until new EnterChannel calls arrive.
        /// </summary>
        void OnDisable()
        {
            _channel = null;
            _channelRefs.Clear();
            _channelOrder.Clear();
        }

        void FixedUpdate()
        {
            if (!DrivenExternally) ApplyBuoyancy(Time.fixedDeltaTime);
        }

        /// <summary>Kaldırma, su sürtünmesi, dalış freni, dik-tutma torku ve açısal hız limitini uygular.</summary>
        public void ApplyBuoyancy(float dt, bool drawForceArrows = false)
        {
            var channel = Current;
            if (_rb == null || channel == null || _points == null || _points.Length == 0) return;

            // The centre of mass is written only once, on the first application in water, so later
            // edits to _centerOfMassY have no effect.
            if (!_comInit)
            {
                _rb.centerOfMass = new Vector3(0f, _centerOfMassY, 0f);
                _comInit = true;
            }

            int n = _points.Length;
            // Hacim = kütle / bodyDensity, noktalara eşit paylaştırılır. Kuvvet = waterDensity × g × hacim × batık oranı.
            float g = Mathf.Abs(Physics.gravity.y);
            float waterDensity = channel.WaterDensity;
            // Example: mass 100, density 450 and 5 points gives 0.0444 m³ per point, or about 436
            // N per fully wet point in water of density 1000. The body settles where the average
            // depthStep is about 450/1000.
            float submergeVol = (DisplacementMass > 0f ? DisplacementMass : _rb.mass) / Mathf.Max(1f, _bodyDensity) / n;

            bool contact = false;
            float wetMax = 0f;
            Vector3 n0 = WaterNormal(channel);

            // Tekne gövdesinde: kanal bir noktada yükseklik vermezse, gövde merkezindeki su yüksekliğinden
            // yüzey eğimiyle tahmin edilir.
            bool boatBodyGuard; float centerWaterHeight;
            // The fallback applies only to boat hulls whose centre has a water height; others
            // simply skip points without a height.
            boatBodyGuard = _boatBody && channel.TryWaterHeight(_rb.position, out _);
            centerWaterHeight = 0f;
            if (boatBodyGuard) channel.TryWaterHeight(_rb.position, out centerWaterHeight);

            for (int i = 0; i < n; i++)
            {
                Vector3 worldPoint = transform.TransformPoint(_points[i]);
                if (!channel.TryWaterHeight(worldPoint, out float waterHeight))
                {
                    if (!boatBodyGuard) continue;
                    Vector3 bbPos = worldPoint - _rb.position;
                    // Solves the plane through the centre height with normal n0 for y at this
                    // point; n0.y is floored at 0.5, which matches the 60° tilt cap.
                    waterHeight = centerWaterHeight - (n0.x * bbPos.x + n0.z * bbPos.z) / Mathf.Max(0.5f, n0.y);
                }
                // Tekne gövdesinde noktalar biraz daha derin sayılır.
                float wet = waterHeight + (_boatBody ? 0.12f : 0f) - worldPoint.y;
                // Dry points add neither lift nor drag.
                if (wet <= 0f) continue;

                contact = true;
                if (wet > wetMax) wetMax = wet;

                // Lift grows linearly until the point is _maxDepth under water and stays constant
                // below that.
                float depthStep = Mathf.Clamp01(wet / _maxDepth);
                float f = waterDensity * g * submergeVol * depthStep;
                _rb.AddForceAtPosition(n0 * f, worldPoint, ForceMode.Force);

                Vector3 localPointVelocity = _rb.GetPointVelocity(worldPoint);

                // Drag opposes the point's full velocity and scales with the same wet volume as
                // the lift, so a deeper point brakes harder.
                _rb.AddForceAtPosition(-localPointVelocity * (_linearDrag * (waterDensity * submergeVol * depthStep)),
                    worldPoint, ForceMode.Force);
            }

            // Example: 0.35 with dt 0.02 multiplies angular velocity by 0.993 each step.
            if (contact && _angularDrag > 0f)
                _rb.angularVelocity *= Mathf.Clamp01(1f - _angularDrag * dt);

            // Dalış freni (_diveBrake): BATIKKEN aşağı hızı, batış oranıyla ölçekli güçle söndürür.
            // Aşağı hız küçükken etkisi yoktur → normal yüzmeyi bozmaz.
            if (_diveBrake > 0f & contact)
            {
                Vector3 dv = _rb.linearVelocity;
                if (dv.y < 0f)
                {
                    // Example: falling at 5 m/s with brake 8 and the deepest point 0.5 m under
                    // (maxDepth 1) gives 20 m/s² upward, and the brake fades as the fall slows.
                    float diveDepth = Mathf.Clamp01(wetMax / _maxDepth);
                    _rb.AddForce(Vector3.up * (-dv.y * _diveBrake * diveDepth), ForceMode.Acceleration);
                }
            }

            // Dik-tutma yay torku: suyla temas varken ya da gövde merkezi sudayken.
            if (_uprightTorque > 0f)
            {
                if (contact || channel.TryWaterHeight(transform.position, out _))
                {
                    Vector3 torque = Vector3.Cross(transform.up, n0);   // dikeyden yüzey normaline döndür
                    float tMag = Mathf.Clamp(torque.magnitude, 0f, 1f) ;
                    // The cross product's length is the sine of the tilt, and Asin turns it back
                    // into an angle. A 30° tilt gives 0.524 rad × 20 ≈ 10.5 rad/s² about the
                    // righting axis.
                    Vector3 yay = tMag > 1e-4f ? (torque / tMag) * (Mathf.Asin(tMag) * _uprightTorque) : Vector3.zero;
                    Vector3 av = _rb.angularVelocity;
                    // Zeroing the world Y component keeps the damping from resisting steering
                    // turns.
                    av.y = 0f; // YAW serbest
                    _rb.AddTorque(yay - av * _uprightDamping, ForceMode.Acceleration);
                }
            }

            // Aşırı dönmeyi kes.
            if (_maxAngularSpeed > 0f)
                _rb.angularVelocity = Vector3.ClampMagnitude(_rb.angularVelocity, _maxAngularSpeed);
        }

        /// <summary>
        /// Also advances the _smoothNormal state, so it must run exactly once per ApplyBuoyancy to
        /// keep the smoothing rate tied to the physics step.
        /// </summary>
        Vector3 WaterNormal(WaterChannel channel)
        {
            Vector3 normal = Vector3.up;
            if (channel != null && !channel.IsFlatSurface)
            {
                // Yerel yüzey eğimi: su yüksekliği farklarından normal.
                float e = 2f;
                Vector3 p = transform.position;
                if (channel.TryWaterHeight(p + new Vector3(e, 0f, 0f), out float hxp) &&
                    channel.TryWaterHeight(p + new Vector3(-e, 0f, 0f), out float hxm) &&
                    channel.TryWaterHeight(p + new Vector3(0f, 0f, e), out float hzp) &&
                    channel.TryWaterHeight(p + new Vector3(0f, 0f, -e), out float hzm))
                {
                    // Central differences over 4 m. A 0.4 m rise from -x to +x gives nx = -0.1,
                    // which tilts the normal away from the higher side. If any of the four samples
                    // fails, the normal stays straight up.
                    float nx = -(hxp - hxm) / (2f * e);
                    float nz = -(hzp - hzm) / (2f * e);
                    normal = new Vector3(nx, 1f, nz).normalized;
                }
            }
            // dik açıyla sınırla
            normal = Vector3.RotateTowards(Vector3.up, normal, _maxSurfaceTilt * Mathf.Deg2Rad, 0f);
            // üslü yumuşatma
            _smoothNormal = Vector3.Slerp(_smoothNormal, normal, _normalSmooth).normalized;
            // Slerp by _normalSmooth per call is an exponential filter. At 0.1, about 10% of the
            // remaining gap closes each physics step.
            return _smoothNormal;
        }

        /// <summary>
        /// Shows each sample point as a small cyan sphere in world space while the object is
        /// selected.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            if (_points == null) return;
            Gizmos.color = Color.cyan;
            for (int i = 0; i < _points.Length; i++)
                Gizmos.DrawWireSphere(transform.TransformPoint(_points[i]), 0.08f);
        }
    }
}
