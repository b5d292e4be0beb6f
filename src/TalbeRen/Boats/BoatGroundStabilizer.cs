using System;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Bot yüzey-hizalama + devrilme-kurtarma + aşırı eğim (tilt) clamp'i.
    ///
    /// ApplyGroundAlign: aşağı ışınla bulunan zemin normaline (MaxTiltDeg ile sınırlı)
    /// PD torku ile hizalar. RecoverIfFlipped: ters dönmüş botu yükseltip düz
    /// doğrultur. ClampTilt: eğim MaxTiltDeg + TiltClampMargin'i aşarsa dönüşü
    /// sınıra doğru slerp'ler ve yatay açısal hızı sönümler.
    /// </summary>
    public class BoatGroundStabilizer
    {
        private readonly Rigidbody _rb;
        private readonly NetworkBoat _boat;
        private readonly LayerMask _surfaceMask;
        private readonly Func<RaycastHit, bool> _isSurfaceHit;
        private readonly RaycastHit[] _hits = new RaycastHit[8];

        // --- Ayarlar
        public bool ConformToGround = true;
        public float AlignSpring = 9.0f;
        public float AlignDamping = 3.0f;
        public float AlignMinUpDot = 0.2f;
        public float MaxTiltDeg = 30f;
        public float FlipUprightDot = -0.25f;
        public float FlipRecoverLift = 1.5f;
        public float TiltClampMargin = 12f;
        public float TiltClampLerp = 0.35f;
        public float WaterProbeAboveHull = 0.45f;
        public float WaterRideHeight = 0.3f;

        public BoatGroundStabilizer(Rigidbody rb, NetworkBoat boat, LayerMask surfaceMask,
            Func<RaycastHit, bool> isSurfaceHit)
        {
            _rb = rb;
            _boat = boat;
            _surfaceMask = surfaceMask;
            _isSurfaceHit = isSurfaceHit;
        }

        public void ApplyGroundAlign(Transform transform)
        {
            if (!ConformToGround || _rb == null)
                return;

            // The probe origin is at least 0.1 m above the pivot.
            float probeAbove = Mathf.Max(0.1f, WaterProbeAboveHull);
            var origin = transform.position + Vector3.up * probeAbove;

            // Zemin normali: bot merkezinden aşağı NON-ALLOC raycast — _surfaceMask'taki
            // ve _isSurfaceHit'i geçen en yakın isabet.
            float maxRay = probeAbove + Mathf.Max(0.05f, WaterRideHeight) + 1.5f;
            // With the defaults the ray is 0.45 + 0.3 + 1.5 = 2.25 m long.
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, maxRay,
                _surfaceMask, QueryTriggerInteraction.Ignore);
            // Hits come back unordered, so the closest accepted hit wins. With no accepted hit, no
            // torque is applied.
            float bestDist = float.PositiveInfinity;
            Vector3 normal = Vector3.up;
            bool found = false;
            // The default AlignMinUpDot of 0.2 rejects surfaces steeper than about 78°.
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                if (!_isSurfaceHit(h))
                    continue;
                // Yeterince yukarı bakmayan (dik) yüzeyler hedef normal sayılmaz.
                if (Vector3.Dot(h.normal, Vector3.up) < AlignMinUpDot)
                    continue;
                if (h.distance < bestDist)
                {
                    bestDist = h.distance;
                    normal = h.normal;
                    found = true;
                }
            }
            if (!found)
                return;

            // Eğim üst sınırı: hedef normal World Up'tan MaxTiltDeg'den fazla
                // SAPMASIN — tek noktadan/kenardan vuruşta ters çevirme olmaz.
            var target = normal;
            if (MaxTiltDeg > 0.01f)
            {
                float maxRad = MaxTiltDeg * Mathf.Deg2Rad;
                float cap = Mathf.Cos(maxRad);
                if (normal.y < cap)
                {
                    // This keeps the normal's horizontal direction and rescales it, so the target
                    // is a unit vector exactly MaxTiltDeg from up. For 30°, y is 0.866 and the
                    // horizontal length is 0.5.
                    float horizLen = Mathf.Sqrt(Mathf.Max(1e-8f, 1f - normal.y * normal.y));
                    float k = Mathf.Sin(maxRad) / horizLen;
                    target = new Vector3(normal.x * k, cap, normal.z * k);
                }
            }

            // PD: mevcut eğimi hedefe DOĞRU eğen yay torku + yatay açısal hızı SÖNÜMLE.
            var localUp = transform.up;
            var relAngVel = _rb.angularVelocity;
            var horizOnly = new Vector3(relAngVel.x, 0f, relAngVel.z);
            var axis = Vector3.Cross(localUp, target);      // sinθ * ekseni
            float sinT = Mathf.Clamp(axis.magnitude, 0f, 1f);
            // Asin turns sinθ back into the angle only up to 90°, so the spring torque stops
            // growing past that tilt.
            var correction = sinT > 0.001f
                ? (axis / sinT) * (Mathf.Asin(sinT) * AlignSpring)
                : Vector3.zero;
            // Acceleration mode ignores mass. Only horizontal angular velocity is damped, so yaw
            // is left free.
            _rb.AddTorque(correction - horizOnly * AlignDamping, ForceMode.Acceleration);
        }

        // Devrilmiş bot (up · world-up <= FlipUprightDot) FlipRecoverLift kadar yükseltilip
        // yatay ileri yönüne düz doğrultulur; hızları sıfırlanır.
        public void RecoverIfFlipped(Transform transform)
        {
            if (_rb == null)
                return;
            // With the default -0.25, recovery starts once up is more than about 104° from world
            // up.
            if (Vector3.Dot(transform.up, Vector3.up) > FlipUprightDot)
                return;
            var f = transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
            var flatRot = Quaternion.LookRotation(f.normalized, Vector3.up);
            var pos = _rb.position + Vector3.up * FlipRecoverLift;
            if (_boat != null)
                _boat.Teleport(pos, flatRot);
            else
            {
                _rb.position = pos;
                _rb.rotation = flatRot;
            }
            // Velocities are cleared after the move, so the boat does not keep tumbling with its
            // pre-flip motion.
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }

        // Eğim tavanı: eğim MaxTiltDeg + TiltClampMargin'i aşarsa dönüş MaxTiltDeg
        // sınırına doğru çekilir.
        public void ClampTilt(Transform transform)
        {
            if (_rb == null)
                return;
            if (MaxTiltDeg <= 0.01f)
                return;
            var currentUp = transform.up;
            float maxRad = MaxTiltDeg * Mathf.Deg2Rad;
            float clampRad = maxRad + TiltClampMargin * Mathf.Deg2Rad;
            float currentRad = Mathf.Acos(Mathf.Clamp(currentUp.y, -1f, 1f));
            // For example, MaxTiltDeg 30 plus a margin of 12 means nothing happens up to 42°, and
            // the pull then aims at 30°.
            if (currentRad <= clampRad)
                return;
            // Mevcut yatay eğim yönünde, MaxTiltDeg sınırındaki hedef up; ani reset
            // DEĞİL, her çağrıda TiltClampLerp oranında slerp.
            float planarLen = (new Vector3(currentUp.x, 0f, currentUp.z)).magnitude;
            Vector3 clampAxis;
            // When the boat is fully upside down there is no horizontal tilt direction, so world
            // up becomes the target.
            if (planarLen > 0.0001f)
                clampAxis = new Vector3(
                    currentUp.x / planarLen * Mathf.Sin(maxRad),
                    Mathf.Cos(maxRad),
                    currentUp.z / planarLen * Mathf.Sin(maxRad));
            else
                clampAxis = Vector3.up;
            // The shortest rotation between the two up vectors is applied in world space. The
            // default TiltClampLerp moves 35% of the way per call, so the boat eases back over
            // several calls.
            var diffRot = Quaternion.FromToRotation(currentUp, clampAxis) * _rb.rotation;
            // Yatay açısal hız yarıya indirilir: aşım/osilasyon sönümlenir.
            _rb.rotation = Quaternion.Slerp(_rb.rotation, diffRot, TiltClampLerp);
            var ang = _rb.angularVelocity;
            ang.x *= 0.5f;
            ang.z *= 0.5f;
            _rb.angularVelocity = ang;
        }
    }
}
